/*
 * Prompts for a user name and password in a modal dialog and keeps remembered credentials in an
 * encrypted file holding one DataTable. The static Vs class holds the key, IV, file name and a
 * lazily loaded table shared by all callers; these are read when the table is first loaded and on
 * every Save. Go offers the pairs GetExisting finds for a location and realm, and when Remember is
 * checked replaces stored rows for that user through AddRow, which saves the whole table.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Drawing;
using QUANEVIK.ZALDETOR.Crypto;

namespace QUANEVIK.ZALDETOR.Forms
	{
	/// <summary>
	/// Summary description for UserPass.
	/// </summary>
	public class UserPass : System.Windows.Forms.Form
		{
		#region Form Designer Variables
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.TextBox textBoxPass;
		private System.Windows.Forms.ComboBox comboBoxUser;
		private System.Windows.Forms.CheckBox checkBoxRemember;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Set only by the OK button; Go returns null whenever the dialog closes any other way.
		/// </summary>
		private bool CompletedOK = false;
		/// <summary>
		/// Stored pairs kept in the same order as comboBoxUser's items, so a combo index selects
		/// its pair here.
		/// </summary>
		private ArrayList aExisting = new ArrayList();
		#endregion
		public class Vs
			{
			public static byte[] Key;
			public static byte[] IV;

			public static string PasswordDatabaseFilename = null;
			/// <summary>
			/// Loaded on first use by GetPasswordTable; stays null while an existing file cannot be
			/// read.
			/// </summary>
			internal static DataTable PasswordTable = null;
			private static object oLock = new object();
			#region Password Table Tables and Fields
			public class TablesNames
				{
				public const string Authentication = "Authentication";
				}
			public class Fields
				{
				public class Authentication
					{
					public const string Location = "Location";
					public const string Realm = "Realm";
					public const string Username = "Username";
					public const string Password = "Password";
					}
				}
			#endregion
			#region Password Database
			/// <summary>
			/// Returns the cached table, loading it under oLock on first use; if no file name is
			/// set or the file is absent, an empty Authentication table is used instead, and if an
			/// existing file fails to load the result is null.
			/// </summary>
			internal static DataTable GetPasswordTable()
				{
				DataTable dt;
				lock(oLock)
					{
					if (null == PasswordTable)
						{
						try
							{
							PasswordTable = Load(PasswordDatabaseFilename, Key, IV);
							}
						catch(Exception e)
							{
							DebugMessages.WriteException(e);
							// An existing file that cannot be read is not replaced; loading is
							// tried again on the next call.
							if (null == PasswordDatabaseFilename || !File.Exists(PasswordDatabaseFilename))
								{
								PasswordTable = CreateAuthenticationTable(null);
								}
							}
						}
					dt = PasswordTable;
					}
				return dt;
				}
			/// <summary>
			/// Create the authentication table.
			/// </summary>
			/// <param name="tablename">Optional. Typically: "Authentication".</param>
			internal static DataTable CreateAuthenticationTable(string Tablename)
				{
				if (null == Tablename)
					{
					Tablename = Vs.TablesNames.Authentication;
					}
				// The four string columns are named by the Fields.Authentication constants, which
				// the filters in Go and GetExisting rely on.
				DataTable dt = new DataTable(Tablename);
				dt.Columns.AddRange(new DataColumn[]
					{
				    new DataColumn(Vs.Fields.Authentication.Location, typeof(string)),
					new DataColumn(Vs.Fields.Authentication.Realm, typeof(string)), 
					new DataColumn(Vs.Fields.Authentication.Username, typeof(string)),
					new DataColumn(Vs.Fields.Authentication.Password, typeof(string)),
					});
				return dt;
				}
			/// <summary>
			/// Load a file that was previously saved with Save below.
			/// </summary>
			/// <param name="Filename">The file to load.</param>
			/// <param name="Key">The encryption key.</param>
			/// <param name="IV">The initialization vector.</param>
			/// <returns>The "Authentication" table.</returns>
			internal static DataTable Load(string Filename, byte[] Key, byte[] IV)
				{
				Stream fileIn = null;
				Stream decryptedData = null;
				try
					{
					fileIn = File.OpenRead(Filename);
					DataSet ds = new DataSet();
					// Decryption and XML errors propagate to the caller after the finally block
					// closes both streams, the decrypted one first.
					decryptedData = DataEnvelope.Decrypt(new CryptoInfo(null, Key, IV), fileIn);
					ds.ReadXml(decryptedData);
					// The DataTableCollection indexer yields null when the XML holds no table of
					// that name.
					return ds.Tables[TablesNames.Authentication];
					}
				finally
					{
					if (null != decryptedData)
                        {
						decryptedData.Close();
                        }
					if (null != fileIn)
                        {
						fileIn.Close();
                        }
					}
				}
			/// <summary>
			/// Saves the data table in encryted form.
			/// Source: http://www.codeproject.com/vb/net/privatedata.asp
			/// </summary>
			/// <param name="dt">The data table to save.</param>
			/// <param name="Filename">The destination file.</param>
			/// <param name="Key"></param>
			/// <param name="IV"></param>
			internal static void Save(System.Data.DataTable dt, string Filename, byte [] Key, byte [] IV)
				{
				// Locking dt serialises saves of the same table; Go reaches Save while already
				// holding this lock, which works because Monitor locks are reentrant.
				lock(dt)
					{
					if (null == Filename)
						{
						Filename = PasswordDatabaseFilename;
						}
					if (null == Key)
						{
						Key = Vs.Key;
						}
					if (null == IV)
						{
						IV = Vs.IV;
						}
					string tempFilename = null;
					Stream fileOut = null;
					try
						{
						DataSet ds = dt.DataSet;
						// A table without a DataSet is wrapped in a new one, which then stays
						// attached to it for later saves.
						if (null == ds)
							{
							ds = new DataSet();
							ds.Tables.Add(dt);
							}
						MemoryStream decryptedData = new MemoryStream();
						ds.WriteXml(decryptedData);
						// Rewind so encryption reads the XML from its start rather than from where
						// WriteXml left the position.
						decryptedData.Position = 0;
						// The encrypted output goes to a temporary file first, so the existing
						// database is deleted and replaced only after encryption has succeeded.
						tempFilename = System.IO.Path.GetTempFileName();
						fileOut = File.Create(tempFilename);
						DataEnvelope.Encrypt(new CryptoInfo(null, Key, IV), decryptedData, fileOut, 16);
						fileOut.Close();
						fileOut = null;
						File.Delete(Filename);
						File.Move(tempFilename, Filename);
						// Clearing the name tells the finally block that the temporary file has
						// been moved and must not be deleted.
						tempFilename = null;
						}
					finally
						{
						if (null != fileOut)
							{
							fileOut.Close();
							}
						if (Stuff.StringHasData(tempFilename))
							{
							File.Delete(tempFilename);
							}
						}
					}
				}
			#endregion
			}
		/// <summary>
		/// Appends one row under the table lock, then rewrites the whole encrypted file.
		/// </summary>
		public static void AddRow(string Location, string Realm, string Username, string Password)
			{
			DataTable dt = Vs.GetPasswordTable();
			DataRow row;
			lock (dt)
				{
				row = dt.NewRow();
				row[Vs.Fields.Authentication.Location] = Location;
				row[Vs.Fields.Authentication.Realm] = Realm;
				row[Vs.Fields.Authentication.Username] = Username;
				row[Vs.Fields.Authentication.Password] = Password;
				dt.Rows.Add(row);
				}
			Vs.Save(dt, null, null, null);
			}
		public class Result 
			{
			public string User;
			public string Pass;
			public bool Remember;
			public Result(string User, string Pass, bool Remember)
				{
				this.User = User;
				this.Pass = Pass;
				this.Remember = Remember;
				}
			}
		public UserPass()
			{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.Icon = null;
			}
		/// <summary>
		/// Escapes a value for use inside a quoted DataTable filter expression.
		/// </summary>
		private static string EscapeFilterValue(string value)
			{
			// Doubles single quotes, so it's becomes it''s and cannot end the quoted literal in a
			// Select filter; null passes through as null.
			return (null == value) ? null : value.Replace("'", "''");
			}
		/// <summary>
		/// Query the user for his User name and Password.
		/// </summary>
		/// <param name="owner">The user's form.</param>
		/// <param name="Title">A title for the query prompt form.</param>
		/// <param name="Message">A message for the query prompt form.</param>
		/// <param name="Location">The location of the JiBe link that the user is trying to access.</param>
		/// <param name="Realm">The realm of the JiBe link that the user is trying to access.</param>
		public static UserPass.Result Go(IWin32Window owner, string Title, string Message, string Location, string Realm) 
			{
			UserPass.Result up = Go(owner, Title, Message, GetExisting(Location, Realm));
			DataTable dt = Vs.GetPasswordTable();
			// Nothing is stored when the dialog was cancelled, Remember is unchecked or no table
			// could be loaded.
			if (null != up && up.Remember && null != dt)
				{
				try
					{
					lock (dt)
						{
						string filter = string.Format
							(
							"{0}='{1}' and {2}='{3}' and {4}='{5}'",
							Vs.Fields.Authentication.Location,	EscapeFilterValue(Location),
							Vs.Fields.Authentication.Realm,		EscapeFilterValue(Realm),
							Vs.Fields.Authentication.Username,	EscapeFilterValue(up.User)
							);
						// For each stored row with the same location, realm and user, an equal
						// password returns up at once with nothing changed, while a different one
						// deletes that row; the new pair is then added and saved.
						foreach (DataRow row in dt.Select(filter))
							{
							if (up.Pass.CompareTo(row[Vs.Fields.Authentication.Password]) == 0)
								{
								return up;
								}
							row.Delete();
							}
						AddRow(Location, Realm, up.User, up.Pass);
						}
					}
				catch(Exception e)
					{
					// Storage failures are logged and the entered credentials are still returned.
					DebugMessages.WriteException(e);
					}
				}
			return up;
			}

		/// <summary>
		/// Query the user for his User name and Password.
		/// </summary>
		/// <param name="owner">The user's form.</param>
		/// <param name="Title">A title for the query prompt form.</param>
		/// <param name="Message">A message for the query prompt form.</param>
		/// <param name="Existing">A list of existing username password pairs. Can be null.</param>
		public static UserPass.Result Go(IWin32Window owner, string Title, string Message, UsernamePassword [] Existing)
			{
			UserPass up = new UserPass();
			up.Text = Title;
			up.labelMessage.Text = Message;
			up.SetExisting(Existing);
			// ShowDialog blocks until the form closes; CompletedOK then tells OK apart from Cancel
			// or the close box.
			up.ShowDialog(owner);
			if (up.CompletedOK)
				{
				// The user name is the combo box text, so a name typed by hand is returned as well
				// as one picked from the list.
				return new Result(up.comboBoxUser.Text, up.textBoxPass.Text, up.checkBoxRemember.Checked);
				}
			return null;
			}
		/// <summary>
		/// Refills the combo box from a sorted copy of Existing, keeping aExisting and the combo
		/// items index-aligned.
		/// </summary>
		public void SetExisting(UsernamePassword [] Existing)
			{
			comboBoxUser.Items.Clear();
			aExisting = (null == Existing) ? new ArrayList() : new ArrayList(Existing);
			aExisting.Sort();
			for(int e = 0; e < aExisting.Count; ++e)
				{
				UsernamePassword up = (UsernamePassword) aExisting[e];
				if (ZALDETOR.Stuff.StringHasNoData(up.Username))
					{
					// Pairs without a user name are removed; stepping e back keeps the next pair
					// from being skipped, e.g. with [a, empty, b] the removal at 1 leaves b at 1,
					// which is visited next.
					aExisting.RemoveAt(e--);
					continue;
					}
				comboBoxUser.Items.Add(up.Username);
				}
			// Clears the designer's placeholder text; selecting index 0 below then raises
			// SelectedIndexChanged, which fills in the first pair's password.
			textBoxPass.Text = "";
			if (0 < comboBoxUser.Items.Count)
				{
				comboBoxUser.SelectedIndex = 0;
				}
			}
		/// <summary>
		/// Returns the stored pairs for a location and realm; on any error the pairs gathered so
		/// far are returned, so the result is never null.
		/// </summary>
		public static UsernamePassword[] GetExisting(string Location, string Realm)
			{
			ArrayList ual = new ArrayList();
			DataTable dt = null;
			try
				{
				dt = Vs.GetPasswordTable();
				string filter;
				lock (dt)
					{
					filter = string.Format
						(
						"{0}='{1}' and {2}='{3}'",
						Vs.Fields.Authentication.Location,	EscapeFilterValue(Location),
						Vs.Fields.Authentication.Realm,		EscapeFilterValue(Realm)
						);
					foreach (DataRow row in dt.Select(filter))
						{
						ual.Add(new UsernamePassword((string) row[Vs.Fields.Authentication.Username], (string) row[Vs.Fields.Authentication.Password]));
						}
					}
				}
			catch(Exception e)
				{
				DebugMessages.WriteException(e);
				}
			return (UsernamePassword[]) ual.ToArray(typeof(UsernamePassword));
			}

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
			{
			if( disposing )
				{
				if (components != null) 
					{
					components.Dispose();
					}
				}
			base.Dispose( disposing );
			}

		/// <summary>
		/// Remember starts checked, so Go stores the entered credentials unless the user clears the
		/// box.
		/// </summary>
		private void InitializeComponent()
			{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UserPass));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labelMessage = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.checkBoxRemember = new System.Windows.Forms.CheckBox();
			this.textBoxPass = new System.Windows.Forms.TextBox();
			this.comboBoxUser = new System.Windows.Forms.ComboBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.pictureBox1.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(320, 60);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// labelMessage
			// 
			this.labelMessage.AutoSize = true;
			this.labelMessage.Location = new System.Drawing.Point(8, 80);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(50, 13);
			this.labelMessage.TabIndex = 1;
			this.labelMessage.Text = "Message";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 116);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(63, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "User name:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(8, 156);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(57, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Password:";
			// 
			// checkBoxRemember
			// 
			this.checkBoxRemember.Checked = true;
			this.checkBoxRemember.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxRemember.Location = new System.Drawing.Point(112, 184);
			this.checkBoxRemember.Name = "checkBoxRemember";
			this.checkBoxRemember.Size = new System.Drawing.Size(160, 24);
			this.checkBoxRemember.TabIndex = 2;
			this.checkBoxRemember.Text = "&Remember my password";
			// 
			// textBoxPass
			// 
			this.textBoxPass.Font = new System.Drawing.Font("Webdings", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.textBoxPass.Location = new System.Drawing.Point(112, 152);
            this.textBoxPass.Name = "textBoxPass";
			this.textBoxPass.PasswordChar = '=';
			this.textBoxPass.Size = new System.Drawing.Size(192, 18);
			this.textBoxPass.TabIndex = 1;
			this.textBoxPass.Text = "textBox1";
			// 
			// comboBoxUser
			// 
			this.comboBoxUser.Location = new System.Drawing.Point(112, 112);
			this.comboBoxUser.Name = "comboBoxUser";
			this.comboBoxUser.Size = new System.Drawing.Size(192, 21);
			this.comboBoxUser.TabIndex = 0;
			this.comboBoxUser.SelectedIndexChanged += new System.EventHandler(this.comboBoxUser_SelectedIndexChanged);
			// 
			// buttonOK
			// 
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonOK.Location = new System.Drawing.Point(144, 232);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 24);
			this.buttonOK.TabIndex = 3;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.buttonCancel.Location = new System.Drawing.Point(232, 232);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(72, 24);
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// UserPass
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(320, 266);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
					this.buttonCancel,
					this.buttonOK,
					this.comboBoxUser,
					this.textBoxPass,
					this.checkBoxRemember,
					this.label2,
					this.label1,
					this.labelMessage,
					this.pictureBox1});
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UserPass";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "UserPass";
			this.ResumeLayout(false);
			}
		#endregion

		#region Code
		private void buttonOK_Click(object sender, System.EventArgs e)
			{
			// Go reads the fields after ShowDialog returns, so the result must be marked before
			// closing.
			this.CompletedOK = true;
			Close();
			}

		private void buttonCancel_Click(object sender, System.EventArgs e)
			{
			CompletedOK = false;
			Close();
			}

		private void comboBoxUser_SelectedIndexChanged(object sender, System.EventArgs e)
			{
			// -1 means no list entry is selected; otherwise the same index picks the pair in
			// aExisting.
			int nx = comboBoxUser.SelectedIndex;
			if (-1 == nx)
				{
				textBoxPass.Text = "";
				return;
				}
			UsernamePassword up = (UsernamePassword) aExisting[nx];
			textBoxPass.Text = up.Password;
			}
		#endregion
		}
	}
