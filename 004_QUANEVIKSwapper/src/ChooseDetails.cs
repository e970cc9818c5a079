/*
 * Builds, and optionally lets the user edit, the list of column entries for a named listing, with
 * each entry's width kept in FN0. Go merges three sources in order: a file under "Details" in the
 * current directory, an object from App's rGeneral, and the sorted extra field names. It fills the
 * dialog's UpDownShowHide, shows the dialog only if asked, then rewrites the file and returns the
 * control on Ok or when no GUI was shown. While the dialog is open, SelectionChanged and
 * nudWidth_ValueChanged keep the selected item's width in iLast.FN0.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;

namespace QUANEVIK.Swapper
{
	public class ChooseDetails : System.Windows.Forms.Form
	{
		public UpDownShowHide upDownShowHide;
		new public class Vs		//version statics
		{
			public static uint DefaultWidth = 80;
		}

		/// <summary>
		/// Keeps the first item seen for each Name in items, in the order first seen, and folds any
		/// later item with that name into it through Merge. For example, file {Size} then resource
		/// {Size, Date} gives items Size, Date.
		/// </summary>
		static void Append
				(ArrayList items, Hashtable htSeen, ICollection colItems)
		{ foreach(UpDownShowHide.Item i in colItems)
		  { UpDownShowHide.Item ie = (UpDownShowHide.Item)Stuff.HashTableFind
				(htSeen, i.Name, null);
		    if(ie == null)
			{ htSeen[i.Name] = i; items.Add(i);
			}
			else ie.Merge(i);
		  }
		}

		public static UpDownShowHide Go(string Name, ICollection ExtraFieldNames, uint DefaultWidth,
			bool ShowGUI)
		{
			ArrayList items = new ArrayList();
			Hashtable htSeen = new Hashtable();
			// One stream variable serves both the load and the save, so the load's finally nulls
			// it and the save's finally closes only the file it created.
			System.IO.Stream str = null;
			string FilePath = Stuff.ConcatPaths(Stuff.ConcatPaths
				(Environment.CurrentDirectory, "Details"), Name);
			try
			{ //load the existing file
				// A missing file is not an error; a failed read is logged and the merge goes on
				// with the next source.
				if(System.IO.File.Exists(FilePath))
				{ str = System.IO.File.OpenRead(FilePath);
					Append(items, htSeen, UpDownShowHide.Item.Load(str));
				}
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
			finally
			{	if(str != null)
				{ str.Close();
					str = null;
				}
			}
			try
			{
				// Any exception from the lookup, the cast or the load is logged, and the list
				// keeps whatever was gathered so far.
				byte[] buf = (byte[])App.Instance().rGeneral.GetObject(Name);
				Append(items, htSeen,
					UpDownShowHide.Item.Load(Raw.Buf2Stream(buf, false)));
			}
			catch(Exception e)
			{
				DebugMessages.WriteException(e);
			}
			//add the recognized extra fields
			if(ExtraFieldNames != null)
			{	string [] names = new string
					[ExtraFieldNames.Count];
				ExtraFieldNames.CopyTo(names,0);
				ArrayList al = new ArrayList(names);
				// Sorting puts new extra fields in alphabetical order after the stored entries;
				// names already present only merge.
				al.Sort();

				ArrayList iExtra = new ArrayList(al.Count);
				foreach(string sName in al)
				{ UpDownShowHide.Item item = new UpDownShowHide.Item
					(sName, false, 0);
					item.FN0 = (long)DefaultWidth;
					iExtra.Add(item);
				}
				Append(items,htSeen, iExtra);
			}
			//show the user configuration interface	
			ChooseDetails x = new ChooseDetails();
			x.upDownShowHide.SetList(items);
			x.Icon = App.Instance().Icon;
			if(ShowGUI)
				x.ShowDialog(App.Instance());
			// FinishedWithOk is set only by the Ok button, so closing the dialog any other way
			// returns null without saving.
			if(x.FinishedWithOk || (!ShowGUI))
			{ //save final arrangement
				try
				{
					System.IO.Directory.CreateDirectory
						(Stuff.GetDirectoryName(FilePath));
					// Delete followed by Create rewrites the file from scratch; File.Delete does
					// not throw when the file is absent.
					System.IO.File.Delete(FilePath);
					str = System.IO.File.Create(FilePath);
					UpDownShowHide.Item.Save(str,x.upDownShowHide.GetList());
					// The finally block still closes the new file before this return completes.
					return x.upDownShowHide;
				}
				catch(Exception e)
				{	DebugMessages.WriteException(e);
				}
				finally
				{	if(str != null)
						str.Close();
					str = null;
				}
			}
			return null;
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label labelExplain;
		private System.Windows.Forms.Label labelDetails;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Label labelWidth;
		private System.Windows.Forms.NumericUpDown nudWidth;
		/// <summary>
		/// The item whose width the spin box currently shows.
		/// </summary>
		UpDownShowHide.Item iLast = null;

		public ChooseDetails()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			upDownShowHide.checkedListBox.SelectedIndexChanged +=
				new EventHandler(this.SelectionChanged);
			nudWidth.Enabled = false;
		}

		void SelectionChanged(object sender, EventArgs args)
		{
			//update the last column
			if(iLast != null)
				iLast.FN0 = Convert.ToInt64(nudWidth.Value);
			//set next up
			UpDownShowHide.Item i =
				(UpDownShowHide.Item)upDownShowHide.checkedListBox.SelectedItem;
			// iLast must point at the new item before Value is set, because that raises
			// ValueChanged, which writes into iLast; otherwise the old item would get the new
			// item's width.
			iLast = i;
			if(i != null)
			{ nudWidth.Value = (decimal)i.FN0;
				nudWidth.Enabled = true;
			}
			else
				nudWidth.Enabled = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.upDownShowHide = new QUANEVIK.ZALDETOR.Forms.UpDownShowHide();
			this.labelExplain = new System.Windows.Forms.Label();
			this.labelDetails = new System.Windows.Forms.Label();
			this.buttonOk = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.labelWidth = new System.Windows.Forms.Label();
			this.nudWidth = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.nudWidth)).BeginInit();
			this.SuspendLayout();
			// 
			// upDownShowHide
			// 
			this.upDownShowHide.Location = new System.Drawing.Point(16, 64);
			this.upDownShowHide.Name = "upDownShowHide";
			this.upDownShowHide.Size = new System.Drawing.Size(336, 336);
			this.upDownShowHide.TabIndex = 0;
			// 
			// labelExplain
			// 
			this.labelExplain.AutoSize = true;
			this.labelExplain.Location = new System.Drawing.Point(16, 8);
			this.labelExplain.Name = "labelExplain";
			this.labelExplain.Size = new System.Drawing.Size(257, 13);
			this.labelExplain.TabIndex = 1;
			this.labelExplain.Text = "Select the details you want to display in this listing.";
			// 
			// labelDetails
			// 
			this.labelDetails.AutoSize = true;
			this.labelDetails.Location = new System.Drawing.Point(16, 40);
			this.labelDetails.Name = "labelDetails";
			this.labelDetails.Size = new System.Drawing.Size(42, 13);
			this.labelDetails.TabIndex = 2;
			this.labelDetails.Text = "Details:";
			// 
			// buttonOk
			// 
			this.buttonOk.Location = new System.Drawing.Point(176, 456);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(80, 24);
			this.buttonOk.TabIndex = 3;
			this.buttonOk.Text = "&Ok";
			this.buttonOk.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(272, 456);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "&Cancel";
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// labelWidth
			// 
			this.labelWidth.AutoSize = true;
			this.labelWidth.Location = new System.Drawing.Point(16, 416);
			this.labelWidth.Name = "labelWidth";
			this.labelWidth.Size = new System.Drawing.Size(185, 13);
			this.labelWidth.TabIndex = 5;
			this.labelWidth.Text = "Width of selected column (in pixels):";
			// 
			// nudWidth
			// 
			this.nudWidth.Increment = new System.Decimal(new int[] {
																	   5,
																	   0,
																	   0,
																	   0});
			this.nudWidth.Location = new System.Drawing.Point(224, 416);
			this.nudWidth.Maximum = new System.Decimal(new int[] {
																	 800,
																	 0,
																	 0,
																	 0});
			this.nudWidth.Name = "nudWidth";
			this.nudWidth.Size = new System.Drawing.Size(48, 20);
			this.nudWidth.TabIndex = 6;
			this.nudWidth.ValueChanged += new System.EventHandler(this.nudWidth_ValueChanged);
			// 
			// ChooseDetails
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(368, 494);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.nudWidth,
																		  this.labelWidth,
																		  this.labelDetails,
																		  this.labelExplain,
																		  this.buttonCancel,
																		  this.buttonOk,
																		  this.upDownShowHide});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ChooseDetails";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Choose Details";
			((System.ComponentModel.ISupportInitialize)(this.nudWidth)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void nudWidth_ValueChanged(object sender, EventArgs e)
		{
			// Keeps the width of the selected column; Ok calls this too, so an edit made just
			// before Ok is kept.
			if(iLast != null)
				iLast.FN0 = Convert.ToInt64(nudWidth.Value);
		}

		bool IsFinished_p = false;
		public bool IsFinished
		{	get
			{	return IsFinished_p;
			}
		}

		bool FinishedWithOk_p = false;
		public bool FinishedWithOk
		{	get
			{	return FinishedWithOk_p;
			}
		}

		private void buttonOk_Click(object sender, EventArgs e)
		{
			nudWidth_ValueChanged(sender, e);
			Finish(true);
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			Finish(false);
		}

		/// <summary>
		/// The flags are set before Close so that Go, reading FinishedWithOk after ShowDialog
		/// returns, sees the outcome.
		/// </summary>
		void Finish(bool Ok)
		{	IsFinished_p = true;
			FinishedWithOk_p = Ok;
			this.Close();
		}

	}
}
