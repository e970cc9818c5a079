using System;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
using QUANEVIK.Servent;
using QUANEVIK.Servent.MetaDataStuff;

namespace QUANEVIK.Swapper
{
	/// <summary>
	/// Summary description for MetaDataEditor.
	/// </summary>
	public class MetaDataEditor
	{
		public readonly SchemaInfo si;

		protected Hashtable DataControls;

		protected bool CanEditForm = false;

		EventHandler h, EDataChanged;
		public event EventHandler TouchedChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				h += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				h -= value;
			}
		}

		#region Properties...
		bool Touched_p = false;
		public bool Touched
		{
			get { return this.Touched_p; }
			set
			{
				// Any assignment stores the value and raises TouchedChanged.
				this.Touched_p = value; 
				if (h != null) 
					h(this, null);
			}
		}
		#endregion Properties...

		public MetaDataEditor(SchemaInfo si)
		{
			EDataChanged = new EventHandler(DataControl_TextChanged);
			this.si = si;
		}

		public void GenerateForm(Control cParent, int x, ref int y, bool CanEditForm)
		{
			// Sources may disable this form as they are only added, and never deleted,
			// from existing not editable sources (think soap?), or for the case when
			// the user has NOT logged in yet.
			this.CanEditForm = CanEditForm && si.sm.UserEditable;

			// DataControls is rebuilt on every call, so PopulateForm and CreateXml only see the
			// most recently generated form.
			DataControls = new Hashtable();

			XmlSchemaForm xsf = new XmlSchemaForm(si.xs);
			xsf.dCreateWhatever = new FormStuff.DCreateWhatever(CreateWhatever);
			xsf.CreateForm(cParent, x, ref y);
		}
		bool IgnoreTextChangedEvents = false;
		public void PopulateForm(string Xml)
		{
			// Filling controls fires TextChanged; this flag keeps a load from marking the form
			// touched.
			IgnoreTextChangedEvents = true;
			MetaDataExtractor.ValueInfo[] vi = MetaDataExtractor.ExtractNameValuePairsFromXml(
				si.Name, Xml);
			foreach (MetaDataExtractor.ValueInfo v in vi)
			{
				Control c = (Control)Stuff.HashTableFind(DataControls, v.Name, null);
				if (c != null)
				{
					c.Text = v.Value.ToString();
				}	
			}
			IgnoreTextChangedEvents = false;
		}
		public string CreateXml(out int values)
		{
			values = 0;
			XmlTextWriter tw = Stuff.XmlTWCreate();
			tw.WriteStartElement(si.Name);
			foreach (DictionaryEntry de in DataControls)
			{
				string Name = (string)de.Key;
				Control c = (Control)de.Value;
				string Value = c.Text.Trim();
				// Blank values after trimming are left out of the XML, and values counts only the
				// attributes written.
				if (Value.Length > 0)
				{
					if (Name.Length > si.Name.Length && Name.StartsWith(si.Name) && Name[si.Name.Length] == '.')
						Name = Name.Substring(si.Name.Length + 1);
					tw.WriteAttributeString(Name, Value);
					values++;
				}
			}

			tw.WriteEndElement();
			string s = Stuff.XmlTWClose(ref tw);
			return s;
		}

		private Control CreateWhatever(Control cParent, string ID, string name, Type t, object options, object val, bool Enabled, int x, ref int y)
		{
			Control cControl = QUANEVIK.ZALDETOR.Forms.FormStuff.CreateWhatever(cParent, ID, name, t, options, val, Enabled, x, ref y);

			Stuff.HashTableAdd(DataControls, ID, cControl);

			// Controls the schema disables stay disabled; others are enabled only when the form
			// can be edited.
			if (Enabled)
				cControl.Enabled = CanEditForm;
			cControl.TextChanged += EDataChanged;
			// Lists change selection without always changing Text, so their selection events are
			// hooked too.
			if (cControl is ComboBox)
				((ComboBox)cControl).SelectedValueChanged += EDataChanged;
			else if (cControl is ListBox)
				((ListBox)cControl).SelectedValueChanged += EDataChanged;

			return cControl;
		}

		private void DataControl_TextChanged(object sender, EventArgs e)
		{
			if (IgnoreTextChangedEvents)
				return;
			this.Touched = true;
		}

		public static string CreateMetaDataHtml(ICollection MetaFieldNames, IFieldApplicator ifa)
		{
			return CreateMetaDataHtml(MetaFieldNames, ifa, null);
		}
		public static string CreateMetaDataHtml(ICollection MetaFieldNames, IFieldApplicator ifa, string AppendedData)
		{
			HtmlInfopane html = new HtmlInfopane();
			html.WriteStart();

			// Thumbnail.
			try
			{
				IAsyncResult iarThumbnail = Thumbnail.BeginGetThumbnail(null, null, App.Instance().serventManager.fs, true, ifa);
				// Blocks until the thumbnail is ready; any failure skips the thumbnail and the
				// panel still builds.
				iarThumbnail.AsyncWaitHandle.WaitOne();
				string ThumbPath = Thumbnail.EndGetThumbnail(iarThumbnail);

				System.Drawing.Image img = System.Drawing.Image.FromFile(ThumbPath);
				int HH, WW, MM;
				HH = img.Width;
				WW = img.Height;
				System.Drawing.Size s = QUANEVIK.Servent.Thumbnail.Vs.ThumbnailSize;
				MM = s.Width;
				// Keep it consistant.
				if (HH > WW)
				{
					WW = (int)(WW * ((double)MM / (double)HH));
					HH = MM;
				}
				else
				{
					HH = (int)(HH * ((double)MM / (double)WW));
					WW = MM;
				}
				img.Dispose();
				// The table is 10 pixels taller than the image to leave a margin around it.
				html.AppendFormat("<table width=100% height={0} class=f><tr><td valign=middle><center>\r\n" + 
					"<img width={1} height={2} src=\"{3}\"/>\r\n" +
					"</center></td></tr></table>\r\n", 
					WW + 10, HH, WW, ThumbPath);
				html.WriteNewline();
			}
			catch (Exception)
			{}
			// Continue.
			string HeaderLast = null;
			bool Opened = false;
			foreach (string RawName in MetaFieldNames)
			{
				object o;
				if (ifa.FieldGet(RawName, out o))
				{
					string HeadName, DataName;
					// Fields are grouped by the part before the dot; a new table opens whenever
					// that prefix changes, so names must arrive sorted by group to keep one table
					// per group.
					Stuff.StringSides(RawName, ".", true, out HeadName, out DataName);
					if (HeadName != HeaderLast)
					{
						if (HeaderLast != null)
						{
							html.WriteTableStop();
							html.WriteNewline();
							Opened = false;
						}
						html.WriteTableStart(System.Web.HttpUtility.HtmlEncode(HeadName));
						HeaderLast = HeadName;
						Opened = true;
					}
					// A field that is present but null still opens its group, but writes no row.
					if (o != null)
						html.WriteTableRowNameValue(System.Web.HttpUtility.HtmlEncode(DataName.Replace("_", " ")), HtmlBreakText(
							o.ToString()));
				}
			}
			
			if (Opened)
				html.WriteTableStop();
			if (Stuff.StringHasData(AppendedData))
			{
				html.WriteNewline();
				html.Append(AppendedData);
			}

			html.WriteStop();

			return html.ToString();
		}


		/// <summary>
		/// Breaks up a line of text into pieces between whitespaces.  This 
		/// thus helps to break up notes, etc, so the HTML is parsed well by
		/// IE.  If this is not done, the text will simply continue past the 
		/// right bound and be mostly unreadable.  Make columns solves this.
		/// </summary>
		/// <param name="s">The input string.</param>
		/// <returns>The output string, HTML formatted.</returns>
		protected static string HtmlBreakText(string s)
		{
			string Output = "";
			int r = 0, LastWhiteSpace = r, LastCopy = r;

			// The algorithm, keep track of where the last space in the string was,
			// at most part of the input buffer is copied represtented by LastCopy.
			for (r = 0 ; r < s.Length ; r++)
			{
				// Inserts a break after 13 characters with no space, e.g. a 20-letter word becomes
				// 13 letters, a br, then 7 letters; each piece is HTML-encoded.
				if (s[r] == ' ')
					LastWhiteSpace = r;
				else if ((r - LastWhiteSpace) > 12)
				{
					Output += System.Web.HttpUtility.HtmlEncode(s.Substring(LastCopy, r - LastCopy + 1)) + "<br>";
					LastCopy = LastWhiteSpace = r + 1;
				}
			}

			Output += System.Web.HttpUtility.HtmlEncode(s.Substring(LastCopy));

			return Output;
		}
	}
}
