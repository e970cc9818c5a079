/*
 * Turns typed text, and optionally a category, a size range and generated metadata fields, into a
 * network query and hands it to the searches page. The constructor builds the standard bar and
 * starts with the advanced area collapsed. The "Adv Search..." toggle shows or hides that area and
 * resizes both this control and its parent. Search reads the criteria and, while that toggle is
 * pressed, the category's MIME expression and the size spinners, then attaches extensions, wraps
 * the query in a filter and registers it. Picking a category rebuilds schema-generated forms in
 * panelMeta, which Translate later turns into XML. The size bounds FileSizeMin and FileSizeMax are
 * shared between Search and Translate.
 */
#region Using Directives
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using QUANEVIK.ZALDETOR;
#endregion

namespace QUANEVIK.Swapper
{
	public class SearchBar : UserControl 
	{
		#region members
		private Label labelSearch;
		private TextBox textBoxSearchCriteria;
        public readonly string MetaSearchSchemaDirectory;
        private GoButton buttonGo;
		/// <summary>
		/// Names of every schema in sis, sorted alphabetically by InitializeExpert and shown in
		/// listBoxSchemas.
		/// </summary>
		protected ArrayList aSchemaNamesSorted;
		/// <summary>
		/// Schema table loaded by InitializeExpert; the schema list handler searches it by name to
		/// show the XSD.
		/// </summary>
		protected Servent.MetaDataStuff.SchemaInfo[] sis;
		/// <summary>
		/// Category token to schemas; each key is read back as a collection of schemas. It stays
		/// null until InitializeExpert runs, and the category handler then skips schema display.
		/// </summary>
		protected HashtableDuplicateIndex hdiCategories;
		/// <summary>
		/// Size bounds written by Search, and by Translate when a FileInfo.Size field is filled in.
		/// </summary>
		private long FileSizeMin;
		private long FileSizeMax;
		/// <summary>
		/// Category to MIME expression, loaded from the rows of SearchTypes.csv.
		/// </summary>
		protected Hashtable htCategoryMimeExpressions = new Hashtable();
		private QUANEVIK.ZALDETOR.Forms.XButton buttonXQ;
		private QUANEVIK.ZALDETOR.Forms.XButton xButtonSep1;
		private System.Windows.Forms.Panel panelStandard;
		private System.Windows.Forms.Panel panelExpert;
		private System.Windows.Forms.Label labelExpert;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textBoxXml;
		private System.Windows.Forms.TextBox textBoxXsd;
		private System.Windows.Forms.ListBox listBoxSchemas;
		private System.Windows.Forms.ListBox listBoxNode;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ListBox listBoxSelect;
		private System.Windows.Forms.ListBox listBoxOps;
		private System.Windows.Forms.Label labelSelect;
		private System.Windows.Forms.Label labelOps;
		private System.Windows.Forms.ListBox listBoxFields;
		private System.Windows.Forms.Label label5;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonValidate;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonTranslate;
		private System.Windows.Forms.Panel panelData;
		private System.Windows.Forms.Panel panelMeta;
		private System.Windows.Forms.Label labelAdvanced;
		private System.Windows.Forms.Panel panelAdvancedControls;
		private System.Windows.Forms.ComboBox comboBoxCategories;
		private QUANEVIK.ZALDETOR.Forms.XButton buttonExpert;
		private System.Windows.Forms.Label labelSearchType;
		private System.Windows.Forms.CheckBox checkBoxAlt;
		private System.Windows.Forms.ListView listViewCategories;
		private System.Windows.Forms.ColumnHeader columnHeaderCat;
		private System.Windows.Forms.ColumnHeader columnHeaderSchemas;
		private System.Windows.Forms.ColumnHeader columnHeaderMime;
		private Label labelMinSize;
		private Label labelMaxSize;
		private NumericUpDown nudMinSize;
		private NumericUpDown nudMaxSize;
		/// <summary>
		/// Control generated for the FileInfo.Mime field, which the category handler fills with the
		/// category's MIME text; HideMeta resets it to null when the generated controls are
		/// removed.
		/// </summary>
		private Control cMime = null;

        public class Vs
        {
            /// <summary>
            /// When false, InitializeAdvanced hides the EXPERT button and the alternate-hit
            /// checkbox.
            /// </summary>
            public static bool ExpertMode = false;
        }

		private System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SearchBar));
		private System.ComponentModel.Container components = null;
		#endregion

		/// <summary>
		/// InitializeComponent must run first, because the later steps read and configure the
		/// controls it creates.
		/// </summary>
		public SearchBar()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		    InitializeMiniAdvanced();
		    JBT.Forms.ControlBar.DoTheRightThing(panelStandard);
            JBT.Forms.ControlBar.DoTheRightThing(panelAdvancedControls);
			// Collapses the control to the standard bar's height before it is first shown.
			HideMeta();
            Theme.Initialize(this);
            labelAdvanced.BackColor = labelExpert.BackColor = Theme.AltColor;
        }

		/// <summary>
		/// Items are sorted alphabetically by name, not by enum value.
		/// </summary>
		public void FillWithEnum(ListBox lb, Type t)
		{
			FillListbox(lb, Enum.GetNames(t));
		}

		/// <summary>
		/// Appends to the list box without clearing it, and each element must be a string because
		/// of the cast in the loop.
		/// </summary>
		public void FillListbox(ListBox lb, ICollection names)
		{
			ArrayList al = new ArrayList(names);
			al.Sort();
			foreach (string s in al)
				lb.Items.Add(s);
		}

		/// <summary>
		/// Builds the category index and the expert lists. Each schema's SearchCategories string is
		/// split on ';' and empty tokens are dropped, so "audio;;video" indexes the schema under
		/// "audio" and "video".
		/// </summary>
		protected void InitializeExpert()
		{
			sis = Servent.MetaDataStuff.MetaDataExtractor.Schemas;
			aSchemaNamesSorted = new ArrayList(sis.Length);
			hdiCategories = new HashtableDuplicateIndex();
			foreach (Servent.MetaDataStuff.SchemaInfo si in sis)
			{
				string[] tokens = si.sm.SearchCategories.Split(';');
				foreach (string s in tokens)
					if (s.Length > 0)
						hdiCategories[s] = si;
				aSchemaNamesSorted.Add(si.Name);
			}


			aSchemaNamesSorted.Sort();

            try
            {
			ListViewItem lvi;
			ArrayList av;
			// One list row per category: the category name, then the names of its schemas joined
			// by ';'. A failure here is only logged, and the remaining steps still run.
			foreach (string key in hdiCategories.Keys) {
				lvi = new ListViewItem();
				av = new ArrayList();
				foreach(Servent.MetaDataStuff.SchemaInfo si in (ICollection)hdiCategories[key]) {
					av.Add(si.Name);
				}
				lvi.SubItems.Add(Format.List(av, ";") );
					lvi.Text = key;
					listViewCategories.Items.Add(lvi);
				}
                }
            catch (Exception e)
            {
				DebugMessages.WriteException(e);
            }			listBoxSchemas.Items.Clear();
			listBoxSchemas.Items.AddRange(aSchemaNamesSorted.ToArray());
			FillWithEnum(listBoxOps, typeof(JBT.MetaBase.Engine.Op));
			FillWithEnum(listBoxSelect, typeof(JBT.MetaBase.Engine.SelectParams));
			FillWithEnum(listBoxNode, typeof(JBT.MetaBase.Engine.Node));
			{
				// Seeds the XML editor with the XML of a sample query so it starts with valid
				// content.
				Servent.Query q = new QUANEVIK.Servent.Query(0, "hello world", null);
				textBoxXml.Text = q.XmlQuery;
			}
		}

        /// <summary>
        /// Loads the category table and sets the size spinners. The embedded SearchTypes.csv bytes
        /// and a path in the current directory go to Stuff.FileReadOrCreate, and whatever bytes it
        /// returns are parsed as CSV: column 0 is the category, column 1 its MIME expression.
        /// </summary>
        protected void InitializeMiniAdvanced()
        {
			byte[] b = (byte []) App.Instance().rGeneral.GetObject("SearchTypes.csv");
			b = Stuff.FileReadOrCreate(Stuff.ConcatPaths(Environment.CurrentDirectory, "SearchTypes.csv"), true, b);
			IList ar = JBT.CSV.ParseText(JBT.Raw.Buf2String(b));
			foreach(IList subar in ar)
			{
				Stuff.HashTableAdd(htCategoryMimeExpressions, subar[0], subar[1]);
			}
			// Category keys are de-duplicated and sorted before they fill the drop-down.
			ArrayList categories = JBT.Stuff.Uniqueify(htCategoryMimeExpressions.Keys);
			categories.Sort();
			this.comboBoxCategories.Items.Clear();
			this.comboBoxCategories.Items.AddRange(categories.ToArray());
			// Both spinners span 0 to long.MaxValue, with min at 0 and max at long.MaxValue, which
			// are the exact values Search treats as "no size limit".
			nudMinSize.Minimum = 0;
			nudMinSize.Maximum = long.MaxValue;
			nudMinSize.Value = nudMinSize.Minimum;
			nudMaxSize.Minimum = 0;
			nudMaxSize.Maximum = long.MaxValue;
			nudMaxSize.Value = nudMaxSize.Maximum;
			buttonExpert.Visible = false;
			checkBoxAlt.Visible = false;
			panelMeta.Hide();
        }

        /// <summary>
        /// Merges schema categories with the CSV categories. It reads hdiCategories.Keys, so
        /// InitializeExpert must already have run.
        /// </summary>
        protected void InitializeAdvanced()
        {
			byte[] b = (byte [])App.Instance().rGeneral.GetObject("SearchTypes.csv");
			b = Stuff.FileReadOrCreate(Stuff.ConcatPaths(Environment.CurrentDirectory, "SearchTypes.csv"), true, b);
			IList ar = JBT.CSV.ParseText(JBT.Raw.Buf2String(b));
			foreach(IList subar in ar)
			{
				Stuff.HashTableAdd(htCategoryMimeExpressions, subar[0], subar[1]);
			}
			ArrayList categories = new ArrayList();
            // "*" is left out because the category handler adds the "*" schemas to every category.
            foreach (string s in hdiCategories.Keys)
                if (s != "*")
                    categories.Add(s);
            foreach (string s in htCategoryMimeExpressions.Keys)
                if (!categories.Contains(s))
                    categories.Add(s);
            categories.Sort();
			this.comboBoxCategories.Items.Clear();
			this.comboBoxCategories.Items.AddRange(categories.ToArray());
			if (!SearchBar.Vs.ExpertMode)
			{
				this.buttonExpert.Visible = false;
				this.checkBoxAlt.Visible = false;
			}
			panelData.Visible = false;
			panelData.VisibleChanged += new EventHandler(panelData_VisibleChanged);
        }

		/// <summary>
		/// Setting -1 and then 0 forces SelectedIndexChanged even when item 0 is already selected,
		/// so the schema forms are rebuilt each time the panel appears. An empty drop-down makes
		/// the 0 assignment throw.
		/// </summary>
		void panelData_VisibleChanged(object sender, EventArgs e)
		{
			if (panelData.Visible)
			{
				comboBoxCategories.SelectedIndex = -1;
				comboBoxCategories.SelectedIndex = 0;
			}
		}

		#region Windows Form Designer generated code
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SearchBar));
			this.labelSearch = new System.Windows.Forms.Label();
			this.textBoxSearchCriteria = new System.Windows.Forms.TextBox();
			this.buttonGo = new QUANEVIK.Swapper.GoButton();
			this.buttonXQ = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.xButtonSep1 = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.panelStandard = new System.Windows.Forms.Panel();
			this.panelData = new System.Windows.Forms.Panel();
			this.panelMeta = new System.Windows.Forms.Panel();
			this.panelAdvancedControls = new System.Windows.Forms.Panel();
			this.checkBoxAlt = new System.Windows.Forms.CheckBox();
			this.labelSearchType = new System.Windows.Forms.Label();
			this.buttonExpert = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.comboBoxCategories = new System.Windows.Forms.ComboBox();
			this.labelAdvanced = new System.Windows.Forms.Label();
			this.buttonValidate = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.listBoxNode = new System.Windows.Forms.ListBox();
			this.listBoxSelect = new System.Windows.Forms.ListBox();
			this.listBoxFields = new System.Windows.Forms.ListBox();
			this.panelExpert = new System.Windows.Forms.Panel();
			this.listViewCategories = new System.Windows.Forms.ListView();
			this.columnHeaderCat = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSchemas = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderMime = new System.Windows.Forms.ColumnHeader();
			this.buttonTranslate = new QUANEVIK.ZALDETOR.Forms.XButton();
			this.listBoxOps = new System.Windows.Forms.ListBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.textBoxXml = new System.Windows.Forms.TextBox();
			this.textBoxXsd = new System.Windows.Forms.TextBox();
			this.listBoxSchemas = new System.Windows.Forms.ListBox();
			this.label2 = new System.Windows.Forms.Label();
			this.labelSelect = new System.Windows.Forms.Label();
			this.labelOps = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.labelExpert = new System.Windows.Forms.Label();
			this.labelMinSize = new System.Windows.Forms.Label();
			this.labelMaxSize = new System.Windows.Forms.Label();
			this.nudMinSize = new System.Windows.Forms.NumericUpDown();
			this.nudMaxSize = new System.Windows.Forms.NumericUpDown();
			this.panelStandard.SuspendLayout();
			this.panelData.SuspendLayout();
			this.panelAdvancedControls.SuspendLayout();
			this.panelExpert.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.nudMinSize)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxSize)).BeginInit();
			this.SuspendLayout();
			// 
			// labelSearch
			// 
			this.labelSearch.Location = new System.Drawing.Point(8, 16);
			this.labelSearch.Name = "labelSearch";
			this.labelSearch.Size = new System.Drawing.Size(40, 16);
			this.labelSearch.TabIndex = 0;
			this.labelSearch.Text = "Search";
			// 
			// textBoxSearchCriteria
			// 
			this.textBoxSearchCriteria.Location = new System.Drawing.Point(56, 16);
			this.textBoxSearchCriteria.Name = "textBoxSearchCriteria";
			this.textBoxSearchCriteria.Size = new System.Drawing.Size(288, 20);
			this.textBoxSearchCriteria.TabIndex = 0;
			this.textBoxSearchCriteria.Text = "";
			this.textBoxSearchCriteria.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxSearchCriteria_KeyPress);
			// 
			// buttonGo
			// 
			this.buttonGo.AutoSize = true;
			this.buttonGo.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonGo.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonGo.Image = ((System.Drawing.Image)(resources.GetObject("buttonGo.Image")));
			this.buttonGo.ImageM = null;
			this.buttonGo.ImageP = null;
			this.buttonGo.ImagePM = null;
			this.buttonGo.Location = new System.Drawing.Point(608, 8);
			this.buttonGo.Name = "buttonGo";
			this.buttonGo.Pressed = false;
			this.buttonGo.Size = new System.Drawing.Size(51, 26);
			this.buttonGo.Style = JBT.Forms.XButton.ButtonStyle.Colors;
			this.buttonGo.TabIndex = 4;
			this.buttonGo.Text = "&Go";
			this.buttonGo.ToolTipText = null;
			this.buttonGo.Click += new System.EventHandler(this.buttonGo_Click);
			// 
			// buttonXQ
			// 
			this.buttonXQ.AutoSize = true;
			this.buttonXQ.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonXQ.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonXQ.Image = null;
			this.buttonXQ.ImageM = null;
			this.buttonXQ.ImageP = null;
			this.buttonXQ.ImagePM = null;
			this.buttonXQ.Location = new System.Drawing.Point(688, 16);
			this.buttonXQ.Name = "buttonXQ";
			this.buttonXQ.Pressed = false;
			this.buttonXQ.Size = new System.Drawing.Size(87, 23);
			this.buttonXQ.Style = JBT.Forms.XButton.ButtonStyle.Shiny;
			this.buttonXQ.TabIndex = 16;
			this.buttonXQ.Text = "Adv Search...";
			this.buttonXQ.ToolTipText = null;
			this.buttonXQ.Click += new System.EventHandler(this.buttonXQ_Click);
			// 
			// xButtonSep1
			// 
			this.xButtonSep1.AutoSize = true;
			this.xButtonSep1.Cursor = System.Windows.Forms.Cursors.Hand;
			this.xButtonSep1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.xButtonSep1.Image = null;
			this.xButtonSep1.ImageM = null;
			this.xButtonSep1.ImageP = null;
			this.xButtonSep1.ImagePM = null;
			this.xButtonSep1.Location = new System.Drawing.Point(664, 8);
			this.xButtonSep1.Name = "xButtonSep1";
			this.xButtonSep1.Pressed = false;
			this.xButtonSep1.Size = new System.Drawing.Size(6, 6);
			this.xButtonSep1.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Separator;
			this.xButtonSep1.TabIndex = 17;
			this.xButtonSep1.TabStop = false;
			this.xButtonSep1.Text = "Sep";
			this.xButtonSep1.ToolTipText = null;
			// 
			// panelStandard
			// 
			this.panelStandard.Controls.AddRange(new System.Windows.Forms.Control[] {
																						this.labelSearch,
																						this.textBoxSearchCriteria,
																						this.buttonGo,
																						this.xButtonSep1,
																						this.buttonXQ});
			this.panelStandard.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelStandard.Name = "panelStandard";
			this.panelStandard.Size = new System.Drawing.Size(795, 48);
			this.panelStandard.TabIndex = 18;
			// 
			// panelData
			// 
			this.panelData.AutoScroll = true;
			this.panelData.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.panelMeta,
																					this.panelAdvancedControls,
																					this.labelAdvanced});
			this.panelData.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelData.Location = new System.Drawing.Point(0, 48);
			this.panelData.Name = "panelData";
			this.panelData.Size = new System.Drawing.Size(795, 400);
			this.panelData.TabIndex = 19;
			// 
			// panelMeta
			// 
			this.panelMeta.AutoScroll = true;
			this.panelMeta.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelMeta.Location = new System.Drawing.Point(0, 72);
			this.panelMeta.Name = "panelMeta";
			this.panelMeta.Size = new System.Drawing.Size(795, 328);
			this.panelMeta.TabIndex = 1;
			// 
			// panelAdvancedControls
			// 
			this.panelAdvancedControls.Controls.AddRange(new System.Windows.Forms.Control[] {
																								 this.nudMaxSize,
																								 this.nudMinSize,
																								 this.labelMaxSize,
																								 this.labelMinSize,
																								 this.checkBoxAlt,
																								 this.labelSearchType,
																								 this.buttonExpert,
																								 this.comboBoxCategories});
			this.panelAdvancedControls.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelAdvancedControls.Location = new System.Drawing.Point(0, 16);
			this.panelAdvancedControls.Name = "panelAdvancedControls";
			this.panelAdvancedControls.Size = new System.Drawing.Size(795, 56);
			this.panelAdvancedControls.TabIndex = 0;
			// 
			// checkBoxAlt
			// 
			this.checkBoxAlt.Location = new System.Drawing.Point(672, 16);
			this.checkBoxAlt.Name = "checkBoxAlt";
			this.checkBoxAlt.Size = new System.Drawing.Size(112, 24);
			this.checkBoxAlt.TabIndex = 23;
			this.checkBoxAlt.Text = "Alt QHit Request";
			// 
			// labelSearchType
			// 
			this.labelSearchType.AutoSize = true;
			this.labelSearchType.Location = new System.Drawing.Point(16, 16);
			this.labelSearchType.Name = "labelSearchType";
			this.labelSearchType.Size = new System.Drawing.Size(53, 13);
			this.labelSearchType.TabIndex = 22;
			this.labelSearchType.Text = "Category:";
			// 
			// buttonExpert
			// 
			this.buttonExpert.AutoSize = true;
			this.buttonExpert.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonExpert.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonExpert.Image = null;
			this.buttonExpert.ImageM = null;
			this.buttonExpert.ImageP = null;
			this.buttonExpert.ImagePM = null;
			this.buttonExpert.Location = new System.Drawing.Point(608, 16);
			this.buttonExpert.Name = "buttonExpert";
			this.buttonExpert.Pressed = false;
			this.buttonExpert.Size = new System.Drawing.Size(64, 23);
			this.buttonExpert.Style = QUANEVIK.ZALDETOR.Forms.XButton.ButtonStyle.Shiny;
			this.buttonExpert.TabIndex = 21;
			this.buttonExpert.Text = "EXPERT";
			this.buttonExpert.ToolTipText = null;
			this.buttonExpert.Click += new System.EventHandler(this.buttonExpert_Click);
			// 
			// comboBoxCategories
			// 
			this.comboBoxCategories.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxCategories.Location = new System.Drawing.Point(80, 16);
			this.comboBoxCategories.Name = "comboBoxCategories";
			this.comboBoxCategories.Size = new System.Drawing.Size(144, 21);
			this.comboBoxCategories.TabIndex = 19;
			this.comboBoxCategories.SelectedIndexChanged += new System.EventHandler(this.comboBoxCategories_SelectedIndexChanged);
			// 
			// labelAdvanced
			// 
			this.labelAdvanced.BackColor = System.Drawing.SystemColors.Highlight;
			this.labelAdvanced.Dock = System.Windows.Forms.DockStyle.Top;
			this.labelAdvanced.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelAdvanced.Name = "labelAdvanced";
			this.labelAdvanced.Size = new System.Drawing.Size(795, 16);
			this.labelAdvanced.TabIndex = 0;
			this.labelAdvanced.Text = "Advanced Search Parameters";
			// 
			// buttonValidate
			// 
			this.buttonValidate.AutoSize = true;
			this.buttonValidate.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonValidate.Dock = System.Windows.Forms.DockStyle.Top;
			this.buttonValidate.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonValidate.Image = null;
			this.buttonValidate.ImageM = null;
			this.buttonValidate.ImageP = null;
			this.buttonValidate.ImagePM = null;
			this.buttonValidate.Location = new System.Drawing.Point(680, 16);
			this.buttonValidate.Name = "buttonValidate";
			this.buttonValidate.Pressed = false;
			this.buttonValidate.Size = new System.Drawing.Size(60, 23);
			this.buttonValidate.Style = JBT.Forms.XButton.ButtonStyle.Colors;
			this.buttonValidate.TabIndex = 29;
			this.buttonValidate.Text = "Validate";
			this.buttonValidate.ToolTipText = null;
			// 
			// listBoxNode
			// 
			this.listBoxNode.Dock = System.Windows.Forms.DockStyle.Left;
			this.listBoxNode.IntegralHeight = false;
			this.listBoxNode.Location = new System.Drawing.Point(472, 16);
			this.listBoxNode.Name = "listBoxNode";
			this.listBoxNode.Size = new System.Drawing.Size(40, 128);
			this.listBoxNode.TabIndex = 24;
			this.listBoxNode.TabStop = false;
			// 
			// listBoxSelect
			// 
			this.listBoxSelect.Dock = System.Windows.Forms.DockStyle.Left;
			this.listBoxSelect.IntegralHeight = false;
			this.listBoxSelect.Location = new System.Drawing.Point(512, 16);
			this.listBoxSelect.Name = "listBoxSelect";
			this.listBoxSelect.Size = new System.Drawing.Size(80, 128);
			this.listBoxSelect.TabIndex = 25;
			this.listBoxSelect.TabStop = false;
			// 
			// listBoxFields
			// 
			this.listBoxFields.Dock = System.Windows.Forms.DockStyle.Left;
			this.listBoxFields.IntegralHeight = false;
			this.listBoxFields.Location = new System.Drawing.Point(592, 16);
			this.listBoxFields.Name = "listBoxFields";
			this.listBoxFields.Size = new System.Drawing.Size(88, 128);
			this.listBoxFields.TabIndex = 27;
			this.listBoxFields.TabStop = false;
			// 
			// panelExpert
			// 
			this.panelExpert.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.listViewCategories,
																					  this.buttonTranslate,
																					  this.buttonValidate,
																					  this.listBoxFields,
																					  this.listBoxSelect,
																					  this.listBoxNode,
																					  this.listBoxOps,
																					  this.label4,
																					  this.label3,
																					  this.textBoxXml,
																					  this.textBoxXsd,
																					  this.listBoxSchemas,
																					  this.label2,
																					  this.labelSelect,
																					  this.labelOps,
																					  this.label5,
																					  this.labelExpert});
			this.panelExpert.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelExpert.Location = new System.Drawing.Point(0, 448);
			this.panelExpert.Name = "panelExpert";
			this.panelExpert.Size = new System.Drawing.Size(795, 320);
			this.panelExpert.TabIndex = 20;
			// 
			// listViewCategories
			// 
			this.listViewCategories.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																								  this.columnHeaderCat,
																								  this.columnHeaderSchemas,
																								  this.columnHeaderMime});
			this.listViewCategories.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listViewCategories.FullRowSelect = true;
			this.listViewCategories.GridLines = true;
			this.listViewCategories.Location = new System.Drawing.Point(680, 62);
			this.listViewCategories.MultiSelect = false;
			this.listViewCategories.Name = "listViewCategories";
			this.listViewCategories.Size = new System.Drawing.Size(115, 82);
			this.listViewCategories.TabIndex = 33;
			this.listViewCategories.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderCat
			// 
			this.columnHeaderCat.Text = "Category";
			this.columnHeaderCat.Width = 120;
			// 
			// columnHeaderSchemas
			// 
			this.columnHeaderSchemas.Text = "Schemas";
			this.columnHeaderSchemas.Width = 320;
			// 
			// columnHeaderMime
			// 
			this.columnHeaderMime.Text = "Mime";
			this.columnHeaderMime.Width = 120;
			// 
			// buttonTranslate
			// 
			this.buttonTranslate.AutoSize = true;
			this.buttonTranslate.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonTranslate.Dock = System.Windows.Forms.DockStyle.Top;
			this.buttonTranslate.ForeColor = System.Drawing.SystemColors.ControlText;
			this.buttonTranslate.Image = null;
			this.buttonTranslate.ImageM = null;
			this.buttonTranslate.ImageP = null;
			this.buttonTranslate.ImagePM = null;
			this.buttonTranslate.Location = new System.Drawing.Point(680, 39);
			this.buttonTranslate.Name = "buttonTranslate";
			this.buttonTranslate.Pressed = false;
			this.buttonTranslate.Size = new System.Drawing.Size(66, 23);
			this.buttonTranslate.Style = JBT.Forms.XButton.ButtonStyle.Colors;
			this.buttonTranslate.TabIndex = 32;
			this.buttonTranslate.Text = "Translate";
			this.buttonTranslate.ToolTipText = null;
			// 
			// listBoxOps
			// 
			this.listBoxOps.Dock = System.Windows.Forms.DockStyle.Left;
			this.listBoxOps.IntegralHeight = false;
			this.listBoxOps.Location = new System.Drawing.Point(432, 16);
			this.listBoxOps.Name = "listBoxOps";
			this.listBoxOps.Size = new System.Drawing.Size(40, 128);
			this.listBoxOps.TabIndex = 23;
			this.listBoxOps.TabStop = false;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(129, -20);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(32, 16);
			this.label4.TabIndex = 31;
			this.label4.Text = "Xsd:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(41, -20);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(56, 16);
			this.label3.TabIndex = 30;
			this.label3.Text = "Schemas:";
			// 
			// textBoxXml
			// 
			this.textBoxXml.AcceptsReturn = true;
			this.textBoxXml.AcceptsTab = true;
			this.textBoxXml.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.textBoxXml.Location = new System.Drawing.Point(432, 144);
			this.textBoxXml.Multiline = true;
			this.textBoxXml.Name = "textBoxXml";
			this.textBoxXml.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxXml.Size = new System.Drawing.Size(363, 176);
			this.textBoxXml.TabIndex = 18;
			this.textBoxXml.Text = "";
			// 
			// textBoxXsd
			// 
			this.textBoxXsd.AcceptsReturn = true;
			this.textBoxXsd.AcceptsTab = true;
			this.textBoxXsd.Dock = System.Windows.Forms.DockStyle.Left;
			this.textBoxXsd.Location = new System.Drawing.Point(128, 16);
			this.textBoxXsd.Multiline = true;
			this.textBoxXsd.Name = "textBoxXsd";
			this.textBoxXsd.ReadOnly = true;
			this.textBoxXsd.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxXsd.Size = new System.Drawing.Size(304, 304);
			this.textBoxXsd.TabIndex = 28;
			this.textBoxXsd.Text = "";
			// 
			// listBoxSchemas
			// 
			this.listBoxSchemas.Dock = System.Windows.Forms.DockStyle.Left;
			this.listBoxSchemas.IntegralHeight = false;
			this.listBoxSchemas.Location = new System.Drawing.Point(0, 16);
			this.listBoxSchemas.Name = "listBoxSchemas";
			this.listBoxSchemas.Size = new System.Drawing.Size(128, 304);
			this.listBoxSchemas.TabIndex = 19;
			this.listBoxSchemas.TabStop = false;
			this.listBoxSchemas.SelectedIndexChanged += new System.EventHandler(this.listBoxSchemas_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(489, -20);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(40, 16);
			this.label2.TabIndex = 21;
			this.label2.Text = "Nodes:";
			// 
			// labelSelect
			// 
			this.labelSelect.Location = new System.Drawing.Point(553, -20);
			this.labelSelect.Name = "labelSelect";
			this.labelSelect.Size = new System.Drawing.Size(40, 16);
			this.labelSelect.TabIndex = 26;
			this.labelSelect.Text = "Select:";
			// 
			// labelOps
			// 
			this.labelOps.Location = new System.Drawing.Point(425, -20);
			this.labelOps.Name = "labelOps";
			this.labelOps.Size = new System.Drawing.Size(32, 16);
			this.labelOps.TabIndex = 20;
			this.labelOps.Text = "Ops:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(617, -20);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(40, 16);
			this.label5.TabIndex = 22;
			this.label5.Text = "Fields:";
			// 
			// labelExpert
			// 
			this.labelExpert.BackColor = System.Drawing.SystemColors.Highlight;
			this.labelExpert.Dock = System.Windows.Forms.DockStyle.Top;
			this.labelExpert.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelExpert.Name = "labelExpert";
			this.labelExpert.Size = new System.Drawing.Size(795, 16);
			this.labelExpert.TabIndex = 1;
			this.labelExpert.Text = "Expert Search Parameters";
			// 
			// labelMinSize
			// 
			this.labelMinSize.AutoSize = true;
			this.labelMinSize.Location = new System.Drawing.Point(232, 16);
			this.labelMinSize.Name = "labelMinSize";
			this.labelMinSize.Size = new System.Drawing.Size(51, 13);
			this.labelMinSize.TabIndex = 24;
			this.labelMinSize.Text = "Min Size:";
			// 
			// labelMaxSize
			// 
			this.labelMaxSize.AutoSize = true;
			this.labelMaxSize.Location = new System.Drawing.Point(416, 24);
			this.labelMaxSize.Name = "labelMaxSize";
			this.labelMaxSize.Size = new System.Drawing.Size(54, 13);
			this.labelMaxSize.TabIndex = 25;
			this.labelMaxSize.Text = "Max Size:";
			// 
			// nudMinSize
			// 
			this.nudMinSize.Location = new System.Drawing.Point(288, 16);
			this.nudMinSize.Name = "nudMinSize";
			this.nudMinSize.TabIndex = 26;
			// 
			// nudMaxSize
			// 
			this.nudMaxSize.Location = new System.Drawing.Point(488, 16);
			this.nudMaxSize.Name = "nudMaxSize";
			this.nudMaxSize.TabIndex = 27;
			// 
			// SearchBar
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panelExpert,
																		  this.panelData,
																		  this.panelStandard});
			this.Name = "SearchBar";
			this.Size = new System.Drawing.Size(795, 800);
			this.panelStandard.ResumeLayout(false);
			this.panelData.ResumeLayout(false);
			this.panelAdvancedControls.ResumeLayout(false);
			this.panelExpert.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.nudMinSize)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nudMaxSize)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void textBoxSearchCriteria_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Enter starts a search, and Handled keeps the text box from processing the carriage
			// return.
			if ('\r' == e.KeyChar)
			{
				SearchFromGUI(true);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Returns false only when the servent is not well connected and autoconnect is off. ShowUI
		/// controls whether the user is also told why.
		/// </summary>
		public bool CheckConnectedness(bool ShowUI)
		{
			bool ok = true;
			if (!App.Instance().serventGnutella.WellConnected && !App.Instance().serventManager.AutoConnect)
			{
				ok = false;
				if (ShowUI)
				{
                    Servent.ServentManager sm = App.Instance().serventManager;
                    string msg = sm.AutoConnect ? "Currently connecting to the network.  \nTry again soon." 
					: "Not presently connecting to network.  \nTurn on autoconnect (in the context menu on the connections page)\n then retry the search.";
					MessageBox.Show(msg, "Search NOT initiated!", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			return ok;
		}

		/// <summary>
		/// HideMeta runs after Search even when Search rejects the input, so the bar always
		/// collapses after an attempt.
		/// </summary>
		protected void SearchFromGUI(bool TranslateFromFormToXML)
		{
			if (!CheckConnectedness(true))
				return;
			Search(TranslateFromFormToXML);
			HideMeta();
		}

        private void Search(bool TranslateFromFormToXML)
        {
            ArrayList extensions = new ArrayList();
            string alternateReturnPath = null;
            string criteria;
            string MimeExpressions = "*/*";
            FileSizeMax = (long)nudMaxSize.Maximum;
            FileSizeMin = (long)nudMinSize.Minimum;
            if (buttonXQ.Pressed)
            {
                MimeExpressions = (string)Stuff.HashTableFind(
                    htCategoryMimeExpressions, comboBoxCategories.Text, MimeExpressions);
                FileSizeMax = (long)nudMaxSize.Value;
                FileSizeMin = (long)nudMinSize.Value;
                if (FileSizeMin > FileSizeMax)
                {
                    long temp = FileSizeMin;
                    FileSizeMin = FileSizeMax;
                    FileSizeMax = temp;
                }
            }
            criteria = textBoxSearchCriteria.Text;

            // extensions is still empty here, so both checks depend only on the criteria length.
            if ((extensions.Count == 0) && (criteria.Length == 0))
            {
                MessageBox.Show(App.Instance(),
                                string.Format(
                                    "You must either enter a search criteria or conduct an advanced search."),
                                "Search criteria not entered");
                return;
            }
            // The message shows MinSearchCriteriaLength - 1; if that length were 3, the text would
            // say "greater than 2" and reject lengths 0 to 2.
            if ((extensions.Count == 0) && (criteria.Length < Servent.Query.Vs.MinSearchCriteriaLength))
            {
                MessageBox.Show(App.Instance(),
                                string.Format(
                                    "Search Criteria string must be greater than {0} characters.",
                                    Servent.Query.Vs.MinSearchCriteriaLength - 1),
                                "Search criteria Too Short");
                return;
            }
            Servent.ServentManager sm = App.Instance().serventManager;
            if ((MimeExpressions != "*/*") || (FileSizeMin > 0) || (FileSizeMax < long.MaxValue))
            {
                Servent.Extensions.ExtensionDataQueryStuff edqf =
                    new QUANEVIK.Servent.Extensions.ExtensionDataQueryStuff();
                edqf.MimeExpressions = MimeExpressions;
                edqf.Min = FileSizeMin;
                edqf.Max = FileSizeMax;
                extensions.Add(Servent.Extensions.ExtensionGGEP.Create(edqf, "Query"));
            }
            if (Servent.Query.Vs.urnFilterDefaultOut != null)
            {
                extensions.Add(Servent.Extensions.ExtensionLegacy.Create(Servent.Query.Vs.urnFilterDefaultOut));
            }
            if (checkBoxAlt.Checked)
            {
                Servent.Extensions.AltQueryHitRequest athr =
                    new Servent.Extensions.AltQueryHitRequest(Servent.Extensions.AltQueryHitRequest.Mode.
                                                                  ReturnHitCount);
                extensions.Add(Servent.Extensions.ExtensionGGEP.Create(athr, "Query"));
            }
			// The same MIME and size bounds are copied into the filter that is registered with the
			// searches page.
			Servent.Query q = new Servent.Query(0,criteria,extensions);
			// Filter
			Servent.QueryFilter qf = new Servent.QueryFilter(sm.queryFilters, q);
			qf.amBanned = sm.amBanned;
            qf.MimeExpressions = MimeExpressions;
            qf.FilterFileSize = true;
            qf.FileSizeMin = FileSizeMin;
            qf.FileSizeMax = FileSizeMax;
			if (alternateReturnPath != null)
				qf.FriendlyName = alternateReturnPath;
			SearchFrameTabPage sftp = App.Instance().PageSearches;
			sftp.AddSearch(qf);
			// Switches to the searches page and clears the box for the next query.
			App.Instance().ActivePage = App.Instance().PageSearches;
			textBoxSearchCriteria.Text = "";
		}

		private void buttonGo_Click(object sender, System.EventArgs e)
		{
			SearchFromGUI(true);
		}

		/// <summary>
		/// Pressed holds the toggle state at click time, so each click alternates between expanding
		/// and collapsing.
		/// </summary>
		private void buttonXQ_Click(object sender, System.EventArgs e)
		{
			if (buttonXQ.Pressed)
				ShowMeta();
			else
				HideMeta();
		}

		/// <summary>
		/// Shrinks this control and its parent to the standard bar and releases both toggles. The
		/// generated metadata controls are removed, so cMime is cleared too, keeping the category
		/// handler from writing to a removed control.
		/// </summary>
		protected void HideMeta()
		{
			this.panelData.Visible = false;
			Height = panelStandard.Height;
			if (Parent != null)
				Parent.Height = Height;
			buttonExpert.Pressed = false;
			buttonXQ.Pressed = false;
			panelMeta.Controls.Clear();
			cMime = null;
		}

		/// <summary>
		/// The data panel is sized to its header plus the advanced row, 16 + 56 = 72 in the
		/// designer sizes, which makes the control 48 + 72 = 120 high.
		/// </summary>
		protected void ShowMeta()
		{
			panelExpert.Hide();
			panelData.Visible = true;
			panelData.Height = labelAdvanced.Height + panelAdvancedControls.Height;
			Height = panelStandard.Height + panelData.Height;
			if (Parent != null)
				Parent.Height = Height;
		}

		/// <summary>
		/// Pressed fills the field list from MBE.Fields and grows the height by panelExpert's
		/// height. Released returns to the advanced-only height through ShowMeta.
		/// </summary>
		private void buttonExpert_Click(object sender, System.EventArgs e)
		{
			if (buttonExpert.Pressed)
			{
				FillListbox(listBoxFields, App.Instance().serventManager.MBE.Fields);
					Height = panelStandard.Height + panelData.Height + panelExpert.Height;
				if (Parent != null)
					Parent.Height = Height;
				return;
			}
			ShowMeta();
		}

		/// <summary>
		/// Shows the XSD of the first schema whose name matches the selection, passed through
		/// Stuff.N2RN. With no match the box stays empty.
		/// </summary>
		private void listBoxSchemas_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			object o = listBoxSchemas.SelectedItem;
			if (o == null || !(o is string))
				return;
			string selected = (string)o;
			this.textBoxXsd.Text = "";
			foreach (Servent.MetaDataStuff.SchemaInfo si in sis)
				if (si.Name == selected) {
					textBoxXsd.Text = Stuff.N2RN(si.Xsd);
					return;
				}
		}

		/// <summary>
		/// Writes the category's MIME text into the generated Mime control, or "" if the category
		/// is not in the table. It then gathers schemas filed under the category or under "*" and
		/// sorts them, so SchemaInfo must be comparable.
		/// </summary>
		private void comboBoxCategories_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			object o = comboBoxCategories.SelectedItem;
			if (o == null || !(o is string))
				return;
			string category = (string)o;
			ArrayList colSchemas = new ArrayList();

			if (cMime != null)
			{
				string mime = (string)Stuff.HashTableFind(htCategoryMimeExpressions, category, "");
				cMime.Text = mime;
			}

			if (hdiCategories != null)
			{
				foreach(string key in hdiCategories.Keys)
				{
					if (key == category || key == "*")
					{
						colSchemas.AddRange((ICollection)hdiCategories[key]);
					}
				}
				colSchemas.Sort();
				DisplaySchemas(colSchemas);
			}
		}

		/// <summary>
		/// Generates one form per schema in panelMeta, starting at 10,10. iX is passed by reference
		/// so CreateForm can advance it, and a further 20 is added between forms. A schema that
		/// fails is logged and skipped.
		/// </summary>
		protected void DisplaySchemas(ICollection colSchemas)
		{
			panelMeta.Controls.Clear();
			int iX = 10;
			int iY = 10;
			foreach(Servent.MetaDataStuff.SchemaInfo si in colSchemas)
			{
				try
				{
					DebugMessages.WriteBlock(Name, si.Xsd);
					JBT.Forms.XmlSchemaForm xsf = new JBT.Forms.XmlSchemaForm(si.xs);
					xsf.dCreateWhatever = new JBT.Forms.FormStuff.DCreateWhatever(CreateWhatever);
					xsf.CreateForm(panelMeta, iY, ref iX);
					iX += 20;
				}
				catch (Exception ex)
				{
					DebugMessages.WriteException(ex);
				}
			}
			// Scrolls back to the top-left so the first generated form is visible.
			panelMeta.AutoScrollPosition = new Point(0,0);
		}
		
		/// <summary>
		/// Factory callback used by XmlSchemaForm. Whole-number types get a NumericQuery whose two
		/// spinners share the type's range from Stuff.NumericMaxMin; all other types go to the
		/// library's default factory.
		/// </summary>
		private Control CreateWhatever(Control cParent, string ID, string name, Type t, object options,
                                       object val, bool Enabled, int x, ref int y)
        {
			Control c;
			if (Stuff.IsTypeNumberWhole(t))
			{
				NumericQuery nq = new NumericQuery();
				decimal max = 0;
				decimal min = 0;
				Stuff.NumericMaxMin(t, out max, out min);
				nq.numericUpDown1.Maximum = nq.numericUpDown2.Maximum = max;
				nq.numericUpDown1.Minimum = nq.numericUpDown2.Minimum = min;
				// An empty-string default becomes 0; any other value must convert to decimal.
				decimal defaultValue = (string.Empty.Equals(val)) ? 0 : Convert.ToDecimal(val);
				nq.numericUpDown1.Value = nq.numericUpDown2.Value = defaultValue;
				nq.labelName.Text = name;
				c = JBT.Forms.FormStuff.FinishingTouches(cParent, nq, ID, Enabled, x, ref y);
			}
			else 
				c = JBT.Forms.FormStuff.CreateWhatever(cParent, ID, name, t, options, val, Enabled, x, ref y);
			if (ID == "FileInfo.Mime")
				cMime = c;
			return c;
		}

		/// <summary>
		/// Builds an XQ XML query from the generated fields. Only names containing '.' count,
		/// labels are skipped, a NumericQuery counts unless its operator is notused, and other
		/// controls count only with non-empty text. With no such field it returns null and both
		/// outputs stay "".
		/// </summary>
		protected string Translate(out string FriendlyName, out string StandardCriteria)
		{
			FriendlyName = StandardCriteria = "";
			ArrayList f = new ArrayList();
			ArrayList g = new ArrayList();

			HashtableDuplicateIndex ht = JBT.Forms.GUIStuff.IndexControlsByName(panelMeta);
			System.Xml.XmlTextWriter xtw = Stuff.XmlTWCreate();
			xtw.WriteStartElement(JBT.MetaBase.Engine.Node.XQ.ToString());
			ArrayList ar = new ArrayList();
			foreach(string s in ht.Keys)
			{
				if (s.Length == 0 || -1 == s.IndexOf("."))
					continue;
				foreach(Control c in (ICollection)ht[s])
				{
					{
						bool DoIt = false;
						if (! (c is Label) ) 
						{
							if (c is NumericQuery)
								DoIt = !(((NumericQuery)c).Op == NumericQuery.Operator.notused);
							else if (c.Text.Length > 0)
								DoIt = true;
							if (DoIt)
								ar.Add(new DictionaryEntry(s,c));
						}
					}
				}
			}
			if (ar.Count == 0)
				return null;
			if (ar.Count > 1)
				xtw.WriteStartElement(JBT.MetaBase.Engine.Node.I.ToString());
			foreach(DictionaryEntry de in ar)
			{
				string key = (string)de.Key;
				Control val = (Control)de.Value;
				xtw.WriteStartElement(JBT.MetaBase.Engine.Node.S.ToString());
				xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.n.ToString(), key);
				if (val is NumericQuery)
				{
					NumericQuery nq = (NumericQuery)val;
					string q = "";
					xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.v.ToString(), nq.numericUpDown1.Text);
					JBT.MetaBase.Engine.Op op = JBT.MetaBase.Engine.Op.eq;
					// For example, FileInfo.Size between 100 and 500 writes n="FileInfo.Size",
					// v="100", o="b", v2="500", adds "FileInfo.Size between 100 AND 500" to the
					// friendly name, and sets FileSizeMin and FileSizeMax to 100 and 500. An
					// unmatched operator stays eq.
					switch(nq.Op)
					{
						case NumericQuery.Operator.between:
							op = JBT.MetaBase.Engine.Op.b;
							q = "between";
							if (key == "FileInfo.Size")
							{
								FileSizeMin = (long)nq.numericUpDown1.Value;
								FileSizeMax = (long)nq.numericUpDown2.Value;
							}
							break;
						case NumericQuery.Operator.eq:
							op = JBT.MetaBase.Engine.Op.eq;
							q = "=";
							if (key == "FileInfo.Size")
								FileSizeMin = FileSizeMax = (long)nq.numericUpDown1.Value;
							break;
						case NumericQuery.Operator.lt:
							op = JBT.MetaBase.Engine.Op.lt;
							q = "<";
							if (key == "FileInfo.Size")
								FileSizeMax = (long)nq.numericUpDown1.Value;
							break;
						case NumericQuery.Operator.gt:
							op = JBT.MetaBase.Engine.Op.gt;
							q = ">";
							if (key == "FileInfo.Size")
								FileSizeMin = (long)nq.numericUpDown1.Value;
							break;
					}
					xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.o.ToString(), op.ToString());
					if (op == JBT.MetaBase.Engine.Op.b)
					{
						xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.v2.ToString(), nq.numericUpDown2.Text);
						f.Add(string.Format("{0} {1} {2} AND {3}", key, q, nq.numericUpDown1.Text, nq.numericUpDown2.Text));
					} else 
						f.Add(string.Format("{0} {1} {2}", key, q, nq.numericUpDown1.Text));
				} else
				{
					// Text values are lower-cased only in the XML. The friendly name and
					// StandardCriteria keep the typed case, and StandardCriteria joins these
					// values with spaces.
					f.Add(string.Format("{0}={1}", key, val.Text));
					g.Add(val.Text);
					xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.v.ToString(), val.Text.ToLower());
					xtw.WriteAttributeString(JBT.MetaBase.Engine.SelectParams.o.ToString(), JBT.MetaBase.Engine.Op.eq.ToString());
				}
				xtw.WriteEndElement();
			}
			if (ar.Count > 1)
				xtw.WriteEndElement();
			xtw.WriteEndElement();
			FriendlyName = Format.List(f, " AND ");
			StandardCriteria = Format.List(g, " ");
			return Stuff.XmlTWClose(ref xtw);
		}

		/// <summary>
		/// Parses the editor text with no XmlResolver, so external references are not fetched, then
		/// runs it through MBE.Select. It returns null on success or the exception thrown, and logs
		/// the outcome either way.
		/// </summary>
		protected Exception ValidateXml()
		{
			string xml = textBoxXml.Text;
			try
			{
				XmlDocument xd = new XmlDocument();
				xd.XmlResolver = null;
				xd.LoadXml(xml);
				App.Instance().serventManager.MBE.Select(xml);
				DebugMessages.WriteBlock("XmlQuery validation succeeded!", xml);
				return null;
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex, "XmlQuery validation failed\n" + xml);
				return ex;
			}
		}
    }
}
