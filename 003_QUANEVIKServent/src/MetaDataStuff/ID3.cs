/*
 * Reads the 128-byte ID3v1 tag stored at the end of a file and exposes its fields. Create opens
 * the file, seeks to the last 128 bytes and reads them into a buffer, keeping the result only if
 * Validate accepts it. Each property decodes its field on demand from the fixed offsets in
 * Offsets, so nothing is parsed until asked. Xml turns a valid tag into a single ID3 element, and
 * ToString falls back to the default text when the tag is not valid.
 */
namespace QUANEVIK.Servent.MetaDataStuff
{
	/// <summary>
	///  Offset  length    value    meaning
	///        0       3      TAG       (ID3)
	///        3      30                 title
	///       33      30                 Artist
	///       63      30                 album
	///       93       4                 year
	///       97      30                 comment
	///      126       1                track number (ID3v1.1) (unsigned char)
	///      127       1            Genre - look at the list below (unsigned char)
	/// </summary>
	/// 
	public class ID3
	{
        /// <summary>
        /// Genre codes in ID3v1 list order, so the raw genre byte casts straight to a name. There
        /// are 80 members, ending at HardRock = 79, and any higher byte has no named member, so
        /// ToString prints the number.
        /// </summary>
        public enum GenreName: byte
        
        {
            Blues,
            ClassicRock,
            Country,
            Dance,
            Disco,
            Funk,
            Grunge,
            Hip_Hop,
            Jazz,
            Metal,
            NewAge,
            Oldies,
            Other,
            Pop,
            RB,
            Rap,
            Reggae,
            Rock,
            Techno,
            Industrial,
            Alternative,
            Ska,
            DeathMetal,
            Pranks,
            Soundtrack,
            Euro_Techno,
            Ambient,
            Trip_Hop,
            Vocal,
            Jazz_Funk,
            Fusion,
            Trance,
            Classical,
            Instrumental,
            Acid,
            House,
            Game,
            SoundClip,
            Gospel,
            Noise,
            AlternRock,
            Bass,
            Soul,
            Punk,
            Space,
            Meditative,
            InstrumentalPop,
            InstrumentalRock,
            Ethnic,
            Gothic,
            Darkwave,
            Techno_Industrial,
            Electronic,
            Pop_Folk,
            Eurodance,
            Dream,
            SouthernRock,
            Comedy,
            Cult,
            Gangsta,
            Top40,
            ChristianRap,
            Pop_Funk,
            Jungle,
            NativeAmerican,
            Cabaret,
            NewWave,
            Psychadelic,
            Rave,
            Showtunes,
            Trailer,
            Lo_Fi,
            Tribal,
            AcidPunk,
            AcidJazz,
            Polka,
            Retro,
            Musical,
            Rock_Roll,
            HardRock
        }

        /// <summary>
        /// Byte offset of each field inside the 128-byte block. Lengths follow from the gaps; for
        /// example, Title runs 30 bytes from 3 to 32.
        /// </summary>
        protected enum Offsets : int
        {
            TAG         = 0,
            Title       = 3,
            Artist      = 33,
            Album       = 63,
            Year        = 93,
            Comment     = 97,
            Track       = 126,
            Genre       = 127
        }

        public  const int ExpectedSize = 128;
        /// <summary>
        /// The properties index straight into this buffer; only Validate checks that it is 128
        /// bytes long.
        /// </summary>
        private readonly byte[] bRaw = null;

        /// <summary>
        /// TAG reads three plain characters, and the text fields use Buf2AsciiSZ over 30 bytes.
        /// Year parses four characters, and Xml writes it only when the result is above 0.
        /// </summary>
        protected string      TAG       { get { return QUANEVIK.ZALDETOR.Raw.Buf2String(bRaw, (int)Offsets.TAG, 3);            } }
        public  string        Title     { get { return QUANEVIK.ZALDETOR.Raw.Buf2AsciiSZ(bRaw, (int)Offsets.Title, 30);        } }
        public  string        Artist    { get { return QUANEVIK.ZALDETOR.Raw.Buf2AsciiSZ(bRaw, (int)Offsets.Artist, 30);       } }
        public  string        Album     { get { return QUANEVIK.ZALDETOR.Raw.Buf2AsciiSZ(bRaw, (int)Offsets.Album, 30);        } }
        protected int           Year      { get { return QUANEVIK.ZALDETOR.Stuff.ParseInt32(QUANEVIK.ZALDETOR.Raw.Buf2String(bRaw, (int)Offsets.Year, 4), 0); 
                                                                    } }
        public  string        Comment   { get { return QUANEVIK.ZALDETOR.Raw.Buf2AsciiSZ(bRaw, (int)Offsets.Comment, 30);      } }
        /// <summary>
        /// Comment reads 30 bytes from offset 97, so it also covers byte 126, which Track returns
        /// as a number (the ID3v1.1 track slot).
        /// </summary>
        public  byte          Track     { get { return bRaw[(int)Offsets.Track];                                       } }
        public  GenreName     Genre     { get { return (GenreName)bRaw[(int)Offsets.Genre];                            } }

        public bool Validate()
        {
            // Both the length and the "TAG" marker must match; a file whose last 128 bytes carry
            // no tag fails here.
            return (bRaw.Length == ExpectedSize) && (TAG == "TAG");
        }

        public ID3(byte[] buf)
        {
            bRaw = buf;
        }

        public static ID3 Create(string Filename)
        {
            ID3 id3 = null;
            System.IO.Stream s = null;
            try 
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(Filename);
                s = System.IO.File.OpenRead(Filename);
                // Some ID3 stuff is appended to end of MP3. We can seamlessly  
                // fold this onto .Net MP3 streams. BUT, functions that require 
                // Length will freak out. We need Length, so we need to open the 
                // seam as a file and grab its 128 bytes from there.

                s.Seek(fi.Length - ID3.ExpectedSize, System.IO.SeekOrigin.Begin);
                // Reads the last 128 bytes; for a 5,000,000-byte file the seek lands at offset
                // 4,999,872.
                byte[] bID3 = new byte[ExpectedSize];
                s.Read(bID3, 0, ExpectedSize);

                id3 = new ID3(bID3);
                if (!id3.Validate())
                    id3 = null;
            } 
            catch (System.Exception ){}
            // Done outside the try, so the stream is closed whether reading succeeded or threw.
            if (s != null) 
                s.Close();
            return id3;
        }
        
        public string Xml
        {
            get 
            {
                // An invalid tag gives null rather than an empty element, and ToString relies on
                // that to fall back.
                if (!Validate())
                    return null;

                System.Xml.XmlTextWriter    xtw;

                xtw = QUANEVIK.ZALDETOR.Stuff.XmlTWCreate();
                xtw.WriteStartDocument();
                xtw.WriteStartElement("ID3");
                if (Title    != null)   xtw.WriteAttributeString("Title",    Title);
                if (Artist   != null)   xtw.WriteAttributeString("Artist",   Artist);
                if (Album    != null)   xtw.WriteAttributeString("Album",    Album);
                if (Year     > 0)       xtw.WriteAttributeString("Year",     Year.ToString());
                // Track and Genre are always written, even when zero; Genre appears as its enum
                // name, or as a number when unnamed.
                xtw.WriteAttributeString("Track", Track.ToString());
                xtw.WriteAttributeString("Genre", Genre.ToString());
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                return QUANEVIK.ZALDETOR.Stuff.XmlTWClose(ref xtw);
            }
        }

        public override string ToString()
        {
            string sXml = Xml;
            if (sXml != null)
                return sXml;
            return base.ToString();
        }
    }
}
